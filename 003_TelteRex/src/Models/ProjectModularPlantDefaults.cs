/*
 * Serializable definitions for reusable plant module templates and for a whole plant program,
 * mapped to camelCase JSON names through explicit property attributes. A template bundles a graph,
 * ports, equipment, parameters with optional bounds, and signal fixtures that pair parameter
 * values with port inputs. A program lists module instances, their connections, water links, I/O
 * instances and local stimuli. Every collection and nested object starts non-null, so a JSON
 * document that omits one leaves it empty rather than null.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed class ProjectPlantModuleTemplate
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("revision")]
    public int Revision { get; set; } = 1;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("moduleType")]
    public string ModuleType { get; set; } = "Plant";

    [JsonPropertyName("graph")]
    public VisualIntegrationGraphDocument Graph { get; set; } = new();

    [JsonPropertyName("ports")]
    public List<ProjectPlantModulePortDefinition> Ports { get; set; } = [];

    [JsonPropertyName("waterPorts")]
    public List<ProjectModuleWaterPort> WaterPorts { get; set; } = [];

    [JsonPropertyName("equipment")]
    public List<ProjectDeviceDefinition> Equipment { get; set; } = [];

    [JsonPropertyName("compressorBehaviors")]
    public Dictionary<string, ProjectModularCompressorBehavior> CompressorBehaviors { get; set; } = [];

    [JsonPropertyName("parameters")]
    public List<ProjectPlantModuleParameterDefinition> Parameters { get; set; } = [];

    [JsonPropertyName("signalFixtures")]
    public List<ProjectPlantModuleSignalFixture> SignalFixtures { get; set; } = [];
}

public sealed class ProjectPlantModuleParameterDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; } = string.Empty;

    [JsonPropertyName("defaultValue")]
    public double DefaultValue { get; set; }

    /// <summary>
    /// Minimum and Maximum are null when no bound is given, so either side can be left open on its
    /// own.
    /// </summary>
    [JsonPropertyName("minimum")]
    public double? Minimum { get; set; }

    [JsonPropertyName("maximum")]
    public double? Maximum { get; set; }
}

public sealed class ProjectPlantModuleSignalFixture
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("parameterValues")]
    public Dictionary<string, double> ParameterValues { get; set; } = [];

    [JsonPropertyName("inputs")]
    public List<ProjectPlantModuleFixtureInput> Inputs { get; set; } = [];
}

public sealed class ProjectPlantModuleFixtureInput
{
    [JsonPropertyName("portName")]
    public string PortName { get; set; } = string.Empty;

    /// <summary>
    /// Value carries no unit of its own; its unit is named by UnitId.
    /// </summary>
    [JsonPropertyName("value")]
    public double Value { get; set; }

    /// <summary>
    /// An input that gives no unitId is read as "unitless".
    /// </summary>
    [JsonPropertyName("unitId")]
    public string UnitId { get; set; } = "unitless";
}

public sealed class ProjectPlantProgramDefinition
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Plant program";

    [JsonPropertyName("revision")]
    public int Revision { get; set; } = 1;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("comments")]
    public List<string> Comments { get; set; } = [];

    [JsonPropertyName("modules")]
    public List<ProjectPlantModuleDefinition> Modules { get; set; } = [];

    [JsonPropertyName("waterRecirculations")]
    public List<ProjectWaterRecirculation> WaterRecirculations { get; set; } = [];

    [JsonPropertyName("connections")]
    public List<ProjectPlantModuleConnectionDefinition> Connections { get; set; } = [];

    [JsonPropertyName("ioInstances")]
    public List<ProjectIoInstanceDefinition> IoInstances { get; set; } = [];

    [JsonPropertyName("waterConnections")]
    public List<ProjectModuleWaterConnection> WaterConnections { get; set; } = [];

    [JsonPropertyName("communication")]
    public ProjectModuleCommunication Communication { get; set; } = new();

    [JsonPropertyName("isLegacyWrapper")]
    public bool IsLegacyWrapper { get; set; }

    [JsonPropertyName("deliveredCoolingBasis")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProjectDeliveredCoolingBasis? DeliveredCoolingBasis { get; set; }

    [JsonPropertyName("localIoStimuli")]
    public List<ProjectLocalIoStimulus> LocalIoStimuli { get; set; } = [];
}
