using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Services;

namespace TelteRex.Models;

/// <summary>
/// The portable project the program saves and opens: the system identity and model, equipment
/// and connections, protocol maps, plant topology, the visual integration graph and the prepared
/// equipment environment. Properties a file does not name keep the defaults below; properties this
/// build does not know are kept in ExtensionData and written back unchanged.
/// </summary>
public sealed class SystemIntegrationProjectPackage
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = string.Empty;

    /// <summary>
    /// Null for a plain machine project; other project kinds, such as a modular plant, name
    /// themselves here.
    /// </summary>
    [JsonPropertyName("projectKind")]
    public string? ProjectKind { get; set; }

    [JsonPropertyName("system")]
    public ProjectSystemIdentity System { get; set; } = new();

    [JsonPropertyName("systemModel")]
    public ProjectSystemModelDefinition SystemModel { get; set; } = new();

    [JsonPropertyName("connections")]
    public List<ProjectConnectionDefinition> Connections { get; set; } = [];

    [JsonPropertyName("devices")]
    public List<ProjectDeviceDefinition> Devices { get; set; } = [];

    [JsonPropertyName("equipmentBindings")]
    public List<ProjectEquipmentBindingDefinition> EquipmentBindings { get; set; } = [];

    [JsonPropertyName("protocol")]
    public ProjectProtocolConfiguration? Protocol { get; set; }

    [JsonPropertyName("plantTopology")]
    public ProjectPlantTopologyDefinition? PlantTopology { get; set; }

    [JsonPropertyName("plantProgram")]
    public ProjectPlantProgramDefinition? PlantProgram { get; set; }

    [JsonPropertyName("integration")]
    public ProjectIntegrationDefinition Integration { get; set; } = new();

    [JsonPropertyName("timingPolicy")]
    public ProjectTimingPolicy TimingPolicy { get; set; } = new();

    [JsonPropertyName("ownership")]
    public ProjectOwnershipConfiguration Ownership { get; set; } = new();

    [JsonPropertyName("visualLayout")]
    public List<ProjectVisualLayoutEntry> VisualLayout { get; set; } = [];

    [JsonPropertyName("systemPointIdentities")]
    public List<string> SystemPointIdentities { get; set; } = [];

    [JsonPropertyName("savedScenarioInputs")]
    public List<ProjectScenarioInput> SavedScenarioInputs { get; set; } = [];

    [JsonPropertyName("protocolInitialInputs")]
    public List<ProjectProtocolInitialInput> ProtocolInitialInputs { get; set; } = [];

    [JsonPropertyName("legacySimulation")]
    public ProjectLegacySimulationSelection LegacySimulation { get; set; } = new();

    [JsonPropertyName("legacyRouteMigration")]
    public ProjectLegacyRouteMigrationDefinition LegacyRouteMigration { get; set; } = new();

    [JsonPropertyName("activationSafety")]
    public ProjectActivationSafetyDefinition? ActivationSafety { get; set; }

    [JsonPropertyName("migrationHistory")]
    public List<ProjectMigrationRecord> MigrationHistory { get; set; } = [];

    [JsonPropertyName("validation")]
    public ProjectValidationStatus Validation { get; set; } = new();

    [JsonPropertyName("equipmentEnvironment")]
    public ProjectEquipmentEnvironment? EquipmentEnvironment { get; set; }

    [JsonPropertyName("preparedSnapshot")]
    public ProjectPreparedSnapshot? PreparedSnapshot { get; set; }

    [JsonPropertyName("systemDesign")]
    public ProjectSystemDesign? SystemDesign { get; set; }

    [JsonPropertyName("plantTest")]
    public ProjectPlantTest? PlantTest { get; set; }

    [JsonPropertyName("referenceTest")]
    public ProjectReferenceTest? ReferenceTest { get; set; }

    [JsonPropertyName("comparisonReference")]
    public ProjectReferenceTest? ComparisonReference { get; set; }

    [JsonPropertyName("controlQualityMonitor")]
    public ProjectControlQualityMonitorDefinition? ControlQualityMonitor { get; set; }

    [JsonPropertyName("displayUnitSystem")]
    public string DisplayUnitSystem { get; set; } = "Engineering";

    [JsonPropertyName("trendPreferences")]
    public ProjectTrendPreferences? TrendPreferences { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>
/// Stable identity of the saved system; Id stays the same across saves while Name and
/// Description may change.
/// </summary>
public sealed class ProjectSystemIdentity
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("createdUtc")]
    public DateTime CreatedUtc { get; set; }

    [JsonPropertyName("modifiedUtc")]
    public DateTime ModifiedUtc { get; set; }
}

/// <summary>
/// Result of the last package validation, one "Severity: Code: Message" line per diagnostic.
/// </summary>
public sealed class ProjectValidationStatus
{
    [JsonPropertyName("validatedUtc")]
    public DateTime? ValidatedUtc { get; set; }

    [JsonPropertyName("passed")]
    public bool Passed { get; set; }

    [JsonPropertyName("diagnostics")]
    public List<string> Diagnostics { get; set; } = [];
}

/// <summary>
/// Saved canvas position of one graph node.
/// </summary>
public sealed class ProjectVisualLayoutEntry
{
    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; } = string.Empty;

    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }

    [JsonPropertyName("isCollapsed")]
    public bool IsCollapsed { get; set; }
}

/// <summary>
/// Fingerprint of the prepared configuration at the time it was saved; a package whose content
/// no longer hashes to ContentSha256 was changed after preparation.
/// </summary>
public sealed class ProjectPreparedSnapshot
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";

    [JsonPropertyName("contentSha256")]
    public string ContentSha256 { get; set; } = string.Empty;

    [JsonPropertyName("applicationVersion")]
    public string ApplicationVersion { get; set; } = string.Empty;

    [JsonPropertyName("savedUtc")]
    public DateTime SavedUtc { get; set; }
}

/// <summary>
/// The equipment preparation embedded in a project, so another PC can restore the compressors,
/// behaviour tables, limits and I/O map without its own files. TableSimulationCsv and the training
/// CSV texts, keyed by their original path, are carried only when the simulation mode needs them.
/// </summary>
public sealed class ProjectEquipmentEnvironment
{
    /// <summary>
    /// Package validation accepts only version "1.0".
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";

    [JsonPropertyName("simulationMode")]
    public string SimulationMode { get; set; } = string.Empty;

    [JsonPropertyName("compressors")]
    public List<CompressorSelectionSettings> Compressors { get; set; } = [];

    [JsonPropertyName("behaviorAssets")]
    public List<ProjectBehaviorAsset> BehaviorAssets { get; set; } = [];

    [JsonPropertyName("runtimeLimits")]
    public List<ProjectCompressorRuntimeLimit> RuntimeLimits { get; set; } = [];

    [JsonPropertyName("ioInitialInputs")]
    public ProjectIoInitialInputs? IoInitialInputs { get; set; }

    [JsonPropertyName("ioPointConfiguration")]
    public ProjectPointConfiguration IoPointConfiguration { get; set; } = new();

    [JsonPropertyName("simulationConfiguration")]
    public SimulationConfiguration? SimulationConfiguration { get; set; }

    [JsonPropertyName("tableSimulationCsv")]
    public string? TableSimulationCsv { get; set; }

    [JsonPropertyName("trainingCsvFiles")]
    public Dictionary<string, string> TrainingCsvFiles { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>
/// The I/O point configuration as its XML text, with the path it was read from.
/// </summary>
public sealed class ProjectPointConfiguration
{
    [JsonPropertyName("sourceFilePath")]
    public string SourceFilePath { get; set; } = string.Empty;

    [JsonPropertyName("xmlContent")]
    public string XmlContent { get; set; } = string.Empty;
}

/// <summary>
/// One effective alarm or fault limit of a compressor, as it stood when the project was saved.
/// </summary>
public sealed class ProjectCompressorRuntimeLimit
{
    [JsonPropertyName("compressorNumber")]
    public int CompressorNumber { get; set; }

    [JsonPropertyName("identity")]
    public CompressorBehaviorIdentity Identity { get; set; } = CompressorBehaviorIdentity.Unknown;

    [JsonPropertyName("alertId")]
    public string AlertId { get; set; } = string.Empty;

    [JsonPropertyName("isAlarmLimit")]
    public bool IsAlarmLimit { get; set; }

    [JsonPropertyName("value")]
    public double Value { get; set; }
}

/// <summary>
/// The system objects, signals and legacy point aliases of a project.
/// </summary>
public sealed class ProjectSystemModelDefinition
{
    [JsonPropertyName("objects")]
    public List<ProjectSystemObjectDefinition> Objects { get; set; } = [];

    [JsonPropertyName("signals")]
    public List<ProjectSystemSignalDefinition> Signals { get; set; } = [];

    [JsonPropertyName("compatibilityAliases")]
    public List<ProjectSystemSignalAliasDefinition> CompatibilityAliases { get; set; } = [];
}

/// <summary>
/// A system object; ParentId is null for a top-level object.
/// </summary>
public sealed class ProjectSystemObjectDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public SystemObjectKind Kind { get; set; }

    [JsonPropertyName("parentId")]
    public string? ParentId { get; set; }

    [JsonPropertyName("physicalMemberCount")]
    public int PhysicalMemberCount { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

/// <summary>
/// A System Signal with its owner, engineering unit and access policies.
/// </summary>
public sealed class ProjectSystemSignalDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("ownerId")]
    public string OwnerId { get; set; } = string.Empty;

    [JsonPropertyName("logicalRole")]
    public string LogicalRole { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public SystemSignalKind Kind { get; set; }

    [JsonPropertyName("category")]
    public SystemPointCategory Category { get; set; }

    [JsonPropertyName("dataType")]
    public SystemPointDataType DataType { get; set; }

    [JsonPropertyName("unitId")]
    public string UnitId { get; set; } = string.Empty;

    [JsonPropertyName("unitSymbol")]
    public string UnitSymbol { get; set; } = string.Empty;

    [JsonPropertyName("dimension")]
    public string Dimension { get; set; } = string.Empty;

    [JsonPropertyName("access")]
    public SystemSignalAccess Access { get; set; }

    [JsonPropertyName("producerPolicy")]
    public SystemSignalProducerPolicy ProducerPolicy { get; set; }

    [JsonPropertyName("commandPolicy")]
    public SystemCommandArbitrationPolicy CommandPolicy { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

/// <summary>
/// Maps a legacy point id onto a System Signal.
/// </summary>
public sealed class ProjectSystemSignalAliasDefinition
{
    [JsonPropertyName("legacyPointId")]
    public string LegacyPointId { get; set; } = string.Empty;

    [JsonPropertyName("signalId")]
    public string SignalId { get; set; } = string.Empty;

    [JsonPropertyName("direction")]
    public SystemSignalAliasDirection Direction { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
}
