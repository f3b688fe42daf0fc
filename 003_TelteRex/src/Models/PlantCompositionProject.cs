/*
 * Plain serializable data for a modular plant project, read and written with System.Text.Json.
 * Most model classes use JsonUnmappedMemberHandling.Disallow, so an unknown JSON property makes
 * deserialization throw, and JsonRequired members must appear in the input.
 * PlantApplicationContext pairs with PlantEquipmentTarget: Target stamps a target with the
 * context's plant and activation ids, and TryResolve walks module, channel and optional device
 * lists to find it. The monitor definition classes instead fix camelCase JSON names per property
 * and accept unknown keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed record PlantModuleContext(string Id, string Name, int Revision, string ContentSha256, IReadOnlyList<PlantChannelContext> Channels);
/// <summary>
/// Target and TryResolve share PlantId and ActivationId, so a target built by one context resolves
/// only against a context carrying the same two ids.
/// </summary>
public sealed record PlantApplicationContext(string PlantId, string Name, string ActivationId, IReadOnlyList<PlantModuleContext> Modules)
{
    /// <summary>
    /// Returns true only when both ids match, a module and a channel with the target's ids exist,
    /// and, if DeviceId is set, that channel holds the device; duplicate ids resolve to the first
    /// match.
    /// </summary>
    public bool TryResolve(PlantEquipmentTarget target, out PlantModuleContext module, out PlantChannelContext channel, out PlantDeviceContext device)
    {
        // Every out parameter is assigned before any early return; callers should read them only
        // after a true result.
        module = null!; channel = null!; device = null!;
        // An empty ActivationId rejects every target, including one made by this context's own
        // Target method, which would carry the same empty id.
        if (string.IsNullOrEmpty(ActivationId) || target.PlantId != PlantId || target.ActivationId != ActivationId) return false;
        // With no matching module, channel also ends up null through the null-conditional, so the
        // next line returns false.
        module = Modules.FirstOrDefault(m => m.Id == target.ModuleId)!; channel = module?.Channels.FirstOrDefault(c => c.Id == target.ChannelId)!;
        // The device lookup runs only when the target names a device; otherwise device stays null.
        if (channel is null) return false; device = target.DeviceId is null ? null! : channel.Devices.FirstOrDefault(d => d.Id == target.DeviceId)!;
        // Example: DeviceId "d1" missing from the channel returns false, yet module and channel
        // remain filled in.
        return target.DeviceId is null || device is not null;
    }
    public PlantEquipmentTarget Target(string moduleId, string channelId, string? deviceId = null) => new(PlantId, ActivationId, moduleId, channelId, deviceId);
}

/// <summary>
/// Both loops start as new instances, and JSON omitting either keeps that default.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed class PlantAssemblyWaterPlan { public PlantAssemblyWaterLoop Evaporator { get; set; } = new(); public PlantAssemblyWaterLoop Condenser { get; set; } = new(); }
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed class PlantAssemblyWaterLoop
{
    public string Arrangement { get; set; } = "Independent"; public double? CommonFlowKgPerSecond { get; set; } public List<string> MachineOrder { get; set; } = new();
    /// <summary>
    /// Neither member is JsonRequired, so a JSON loop without these keys leaves them null despite
    /// the non-nullable types, and code reading them must allow for that.
    /// </summary>
    public AssemblyHydraulicPlan Hydraulics { get; set; } = null!;
    public AssemblySharedTowerPlan SharedTower { get; set; } = null!;
    /// <summary>
    /// Null values are left out on write, so a loop without a service or design section serializes
    /// without those keys.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AssemblyWaterServicePlan? Service { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AssemblyLoopDesign? Design { get; set; }
}
/// <summary>
/// Missing JSON properties keep these initializer values; for example, a plan without
/// ShutoffPressureKpa reads as 100.0 and with no Branches gets an empty list.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed class AssemblyHydraulicPlan { public string PumpMachineId { get; set; } = ""; public string PumpPointId { get; set; } = ""; public double ShutoffPressureKpa { get; set; } = 100.0; public double PumpCurveResistance { get; set; } = 0.002; public double CommonResistance { get; set; } = 0.002; public double MinimumProofFlowKgPerSecond { get; set; } = 0.1; public List<AssemblyHydraulicBranch> Branches { get; set; } = new(); }
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed class AssemblyHydraulicBranch { public string MachineId { get; set; } = ""; public double Resistance { get; set; } = 0.004; public string IsolationPointId { get; set; } = ""; }
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed class AssemblySharedTowerPlan { public string OwnerMachineId { get; set; } = ""; public int TowerNumber { get; set; } = 1; public double BasinMassKg { get; set; } = 10000.0; public double InitialTemperatureCelsius { get; set; } = 29.5; public double ConductanceKwPerKelvin { get; set; } = 200.0; }
/// <summary>
/// The five JsonRequired members must be present in any deserialized project; their initializers
/// only matter for projects created in code.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed class PlantCompositionProject
{
    [JsonRequired] public string ProjectKind { get; set; } = "modular-plant";
    [JsonRequired] public string SchemaVersion { get; set; } = "1.0";
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    [JsonRequired] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonRequired] public string Name { get; set; } = "My modular plant";
    [JsonRequired] public List<PlantMachineSnapshot> Machines { get; set; } = new();
    public List<PlantWaterPath> WaterPaths { get; set; } = new();
    public List<PlantMachineSignalLink> SignalLinks { get; set; } = new();
    /// <summary>
    /// ModuleControls is omitted when null, whereas WaterAssembly carries no ignore condition and
    /// is written as an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public AssemblyModuleControlPlan? ModuleControls { get; set; }
    public PlantAssemblyWaterPlan? WaterAssembly { get; set; }
}
/// <summary>
/// The machine's own project is carried as a JSON string in ProjectJson, so it is stored as text
/// here rather than as nested objects.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed class PlantMachineSnapshot
{
    [JsonRequired] public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");
    [JsonRequired] public string Name { get; set; } = string.Empty;
    [JsonRequired] public int Revision { get; set; } = 1;
    public List<PlantCompressorExecution> CompressorExecution { get; set; } = new();
    public string SourceFileName { get; set; } = string.Empty;
    public string SourceSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Holds construction time only until deserialization overwrites it with a stored value.
    /// </summary>
    public DateTime ImportedUtc { get; set; } = DateTime.UtcNow;
    [JsonRequired] public string ProjectJson { get; set; } = string.Empty;
    [JsonRequired] public string ContentSha256 { get; set; } = string.Empty;
}
/// <summary>
/// JsonRequired on a nullable property requires the key to be present, but an explicit null
/// satisfies it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed class PlantCompressorExecution
{
    [JsonRequired] public string DeviceId { get; set; } = "";
    [JsonRequired] public Dictionary<string,PlantCompressorCommandSource> Commands { get; set; } = new();
    [JsonRequired] public string AssetSha256 { get; set; } = "";
    [JsonRequired] public int? AssetCompressorNumber { get; set; }
    [JsonRequired] public CompressorBehaviorTableSourceMode AssetSourceMode { get; set; }
    [JsonRequired] public double? MaximumCommandAgeSeconds { get; set; }
}
/// <summary>
/// Invert is required, so a source cannot omit it and fall back to false.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed class PlantCompressorCommandSource { [JsonRequired] public string Kind { get; set; } = ""; [JsonRequired] public string Id { get; set; } = ""; [JsonRequired] public bool Invert { get; set; } }
/// <summary>
/// Without Disallow, unknown keys are ignored here, and the explicit names keep the JSON keys
/// camelCase whatever naming policy the serializer uses.
/// </summary>
public sealed class ProjectControlQualityMonitorDefinition
{
    [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = "1.0";
    [JsonPropertyName("userWindow")] public bool UserWindow { get; set; }
    [JsonPropertyName("windowSeconds")] public double WindowSeconds { get; set; } = 60;
    [JsonPropertyName("activePlanSignature")] public string ActivePlanSignature { get; set; } = string.Empty;
    [JsonPropertyName("validatedTestHash")] public string ValidatedTestHash { get; set; } = string.Empty;
    [JsonPropertyName("validatedTestName")] public string ValidatedTestName { get; set; } = string.Empty;
    [JsonPropertyName("testSchedule")] public string TestSchedule { get; set; } = string.Empty;
    [JsonPropertyName("groups")] public List<ProjectMonitorGroupDefinition> Groups { get; set; } = new();
}
public sealed class ProjectMonitorGroupDefinition
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
    [JsonPropertyName("moduleId")] public string ModuleId { get; set; } = string.Empty;
    [JsonPropertyName("responseToleranceNormalized")] public double ResponseToleranceNormalized { get; set; } = .05;
    [JsonPropertyName("points")] public List<ProjectMonitorPointDefinition> Points { get; set; } = new();
}
public sealed class ProjectMonitorPointDefinition
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// SourceKind is a plain string; nothing in these classes limits it to the values in
    /// PlantMonitorSourceKinds.
    /// </summary>
    [JsonPropertyName("sourceKind")] public string SourceKind { get; set; } = PlantMonitorSourceKinds.GraphNode;
    [JsonPropertyName("graphNodeId")] public string GraphNodeId { get; set; } = string.Empty;
    [JsonPropertyName("systemPointId")] public string SystemPointId { get; set; } = string.Empty;
    [JsonPropertyName("semanticRole")] public string SemanticRole { get; set; } = PlantMonitorSemanticRoles.Process;
    [JsonPropertyName("unitId")] public string UnitId { get; set; } = "unitless";
    /// <summary>
    /// Without stored bounds, a point ranges from 0 to 100.
    /// </summary>
    [JsonPropertyName("minimum")] public double Minimum { get; set; }
    [JsonPropertyName("maximum")] public double Maximum { get; set; } = 100;
    [JsonPropertyName("userRange")] public bool UserRange { get; set; }
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    /// <summary>
    /// Each optional test value reads as null when its key is absent.
    /// </summary>
    [JsonPropertyName("referenceValue")] public double? ReferenceValue { get; set; }
    [JsonPropertyName("testMinimum")] public double? TestMinimum { get; set; }
    [JsonPropertyName("testMaximum")] public double? TestMaximum { get; set; }
    [JsonPropertyName("testTarget")] public double? TestTarget { get; set; }
    [JsonPropertyName("signalType")] public ReusableSignalType SignalType { get; set; }
    [JsonPropertyName("testNotes")] public string TestNotes { get; set; } = string.Empty;
}
public static class PlantMonitorSourceKinds
{
    public const string GraphNode = "GraphNode",SystemPoint = "SystemPoint",Reference = "Reference";
    /// <summary>
    /// All lists the constants in declaration order, so a new kind must be added both as a constant
    /// and here.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [GraphNode,SystemPoint,Reference];
}
public static class PlantMonitorSemanticRoles
{
    public const string Command = "Command",Proof = "Proof",Target = "Target",Response = "Response",Process = "Process",Limit = "Limit";
    /// <summary>
    /// All holds the six roles in the same order as the constants above.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Command,Proof,Target,Response,Process,Limit];
}
/// <summary>
/// A sample carries the raw value alongside its normalized form and the point quality at a
/// simulation timestamp.
/// </summary>
public sealed record PlantMonitorSample(
    DateTime SimulationTimestampUtc,double Value,double NormalizedValue,SystemPointQuality Quality);
