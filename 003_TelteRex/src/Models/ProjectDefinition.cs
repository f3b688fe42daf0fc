/*
 * JSON-mapped project definitions for plant modules. Each module instance carries identity,
 * template origin, management mode and node namespace, plus applied parameters and its own graph,
 * ports, water ports, equipment, compressor behaviors and logical role bindings. A connection
 * joins a source module's port to a target module's port under a link id. A role binding ties a
 * role and direction either to a named point or to a raw register binding with a codec and
 * optional bit index, along with a data type, adapter, node and dimension. Two static classes hold
 * the string constants for management modes and port directions.
 */
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Models;

public sealed class ProjectPlantModuleDefinition
{
    /// <summary>
    /// Each property has an explicit camelCase JSON name, so renaming the C# property leaves the
    /// stored format unchanged, while editing the name string changes which key is read and
    /// written.
    /// </summary>
    [JsonPropertyName("instanceId")]
    public string InstanceId { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Module type defaults to "Legacy" and management mode to Wizard. When System.Text.Json reads
    /// a document that lacks these keys, the initializer values are kept.
    /// </summary>
    [JsonPropertyName("moduleType")]
    public string ModuleType { get; set; } = "Legacy";

    [JsonPropertyName("templateId")]
    public string TemplateId { get; set; } = string.Empty;

    [JsonPropertyName("templateRevision")]
    public int TemplateRevision { get; set; } = 1;

    [JsonPropertyName("managementMode")]
    public string ManagementMode { get; set; } = PlantModuleManagementModes.Wizard;

    [JsonPropertyName("nodeNamespace")]
    public string NodeNamespace { get; set; } = string.Empty;

    /// <summary>
    /// Left out of written JSON when null, so modules with no assembly origin carry no key for it.
    /// </summary>
    [JsonPropertyName("assemblyOrigin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ModuleAssemblyOrigin? AssemblyOrigin { get; set; }

    [JsonPropertyName("appliedParameterValues")]
    public Dictionary<string, double> AppliedParameterValues { get; set; } = new();

    [JsonPropertyName("graph")]
    public VisualIntegrationGraphDocument Graph { get; set; } = new();

    [JsonPropertyName("ports")]
    public List<ProjectPlantModulePortDefinition> Ports { get; set; } = new();

    [JsonPropertyName("waterPorts")]
    public List<ProjectModuleWaterPort> WaterPorts { get; set; } = new();

    [JsonPropertyName("equipment")]
    public List<ProjectDeviceDefinition> Equipment { get; set; } = new();

    /// <summary>
    /// Compressor behaviors are keyed with the default comparer, so unlike some other maps here,
    /// their keys are case-sensitive.
    /// </summary>
    [JsonPropertyName("compressorBehaviors")]
    public Dictionary<string, ProjectModularCompressorBehavior> CompressorBehaviors { get; set; } = new();

    [JsonPropertyName("roleBindings")]
    public List<ProjectLogicalRoleBinding> RoleBindings { get; set; } = new();
}

public sealed class ProjectPlantModuleConnectionDefinition
{
    [JsonPropertyName("linkId")]
    public string LinkId { get; set; } = string.Empty;

    [JsonPropertyName("sourceModuleId")]
    public string SourceModuleId { get; set; } = string.Empty;

    [JsonPropertyName("sourcePort")]
    public string SourcePort { get; set; } = string.Empty;

    [JsonPropertyName("targetModuleId")]
    public string TargetModuleId { get; set; } = string.Empty;

    [JsonPropertyName("targetPort")]
    public string TargetPort { get; set; } = string.Empty;

    [JsonPropertyName("comment")]
    public string? Comment { get; set; }
}

public sealed class ProjectLogicalRoleBinding
{
    [JsonPropertyName("roleId")]
    public string RoleId { get; set; } = string.Empty;

    /// <summary>
    /// Direction and source kind are free strings that default to "Input" and "NamedPoint"; nothing
    /// in this type restricts them to the values in PlantModulePortDirections.
    /// </summary>
    [JsonPropertyName("direction")]
    public string Direction { get; set; } = "Input";

    [JsonPropertyName("pointId")]
    public string PointId { get; set; } = string.Empty;

    [JsonPropertyName("sourceKind")]
    public string SourceKind { get; set; } = "NamedPoint";

    /// <summary>
    /// Raw binding, codec and bit index are nullable with no default, so a binding to a named point
    /// can leave all three unset.
    /// </summary>
    [JsonPropertyName("rawBinding")]
    public RawRegisterBinding? RawBinding { get; set; }

    [JsonPropertyName("rawCodec")]
    public RawCodecConfiguration? RawCodec { get; set; }

    [JsonPropertyName("bitIndex")]
    public int? BitIndex { get; set; }

    [JsonPropertyName("dataType")]
    public SystemPointDataType DataType { get; set; }

    [JsonPropertyName("protocolAdapterId")]
    public string ProtocolAdapterId { get; set; } = string.Empty;

    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; } = string.Empty;

    /// <summary>
    /// Dimension is a plain string that defaults to "None".
    /// </summary>
    [JsonPropertyName("dimension")]
    public string Dimension { get; set; } = "None";
}

public static class PlantModuleManagementModes
{
    public const string Wizard = "Wizard";
    public const string Detached = "Detached";
    public const string Legacy = "Legacy";

    /// <summary>
    /// Collects the three mode constants in declaration order. The values are case-sensitive
    /// strings, so how a stored value matches this list depends on the comparer the caller uses.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Wizard, Detached, Legacy];
}

public static class PlantModulePortDirections
{
    public const string Input = "Input";
    public const string Output = "Output";

    /// <summary>
    /// Holds the two direction constants, Input then Output, under the same case-sensitivity caveat
    /// as the management modes.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Input, Output];
}
