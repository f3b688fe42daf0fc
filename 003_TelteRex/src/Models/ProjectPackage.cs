/*
 * Defines the serializable data types that make up a project package: devices, protocol channels,
 * map profiles and map entries, the integration graph, timing, output ownership, scenario inputs,
 * legacy simulation choice, migration history and activation safety settings, plus the records
 * used to report validation. Every persisted property carries an explicit JsonPropertyName, so
 * renaming a C# property does not change the stored field name. Property initializers act as the
 * values used when a field is missing from the JSON, because the serializer only assigns
 * properties that appear in the input. The types hold data only; building, saving and checking
 * them happens elsewhere.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// UnitId is a nullable byte, so null means no unit is set, and JSON numbers outside 0 to 255 fail
/// deserialization instead of wrapping.
/// </summary>
public sealed class ProjectDeviceDefinition
{
    [JsonPropertyName("stableId")]
    public string StableId { get; set; } = string.Empty;

    [JsonPropertyName("connectionId")]
    public string ConnectionId { get; set; } = string.Empty;

    [JsonPropertyName("unitId")]
    public byte? UnitId { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("deviceKind")]
    public string DeviceKind { get; set; } = string.Empty;

    [JsonPropertyName("capabilities")]
    public List<EquipmentDeviceCapability> Capabilities { get; set; } = [];

    [JsonPropertyName("equipmentProfileId")]
    public string EquipmentProfileId { get; set; } = string.Empty;

    [JsonPropertyName("equipmentProfileRevision")]
    public int? EquipmentProfileRevision { get; set; }

    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    [JsonPropertyName("builtInTemplateId")]
    public string BuiltInTemplateId { get; set; } = string.Empty;

    /// <summary>
    /// Unlike EquipmentProfileRevision, which may be null, the template revision is never absent
    /// and starts at 1.
    /// </summary>
    [JsonPropertyName("builtInTemplateRevision")]
    public int BuiltInTemplateRevision { get; set; } = 1;

    /// <summary>
    /// The case-insensitive comparer applies to dictionaries created in code; under the
    /// serializer's default replace handling a deserialized dictionary is a new instance with the
    /// default comparer.
    /// </summary>
    [JsonPropertyName("deviceMapOverrides")]
    public Dictionary<string, string> DeviceMapOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ProjectProtocolConfiguration
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";

    [JsonPropertyName("channels")]
    public List<ProjectProtocolChannelDefinition> Channels { get; set; } = [];

    [JsonPropertyName("mapProfiles")]
    public List<ProjectProtocolMapProfileDefinition> MapProfiles { get; set; } = [];

    [JsonPropertyName("endpoints")]
    public List<ProjectProtocolEndpointDefinition> Endpoints { get; set; } = [];
}

/// <summary>
/// All lists the four constants in declaration order, so code can use it to check or offer a source
/// type.
/// </summary>
public static class ProtocolMapProfileSourceTypes
{
    public const string ApplicationReference = "ApplicationReference";
    public const string Manufacturer = "Manufacturer";
    public const string Customer = "Customer";
    public const string Custom = "Custom";
    public static IReadOnlyList<string> All { get; } =
    [
        ApplicationReference, Manufacturer, Customer, Custom
    ];
}

public sealed class ProjectProtocolMapEntryDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("signalId")]
    public string SignalId { get; set; } = string.Empty;

    [JsonPropertyName("signalRole")]
    public string SignalRole { get; set; } = string.Empty;

    [JsonPropertyName("equipmentPointRole")]
    public string EquipmentPointRole { get; set; } = string.Empty;

    /// <summary>
    /// Omitted on write when the enum holds its default (zero) member, so files stay unchanged for
    /// entries that never set a source.
    /// </summary>
    [JsonPropertyName("valueSource")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ProtocolMapEntryValueSource ValueSource { get; set; }

    /// <summary>
    /// Written only when a value is present; null and absent both read back as null.
    /// </summary>
    [JsonPropertyName("constantValue")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ConstantValue { get; set; }

    [JsonPropertyName("flow")]
    public ProtocolProjectionFlow Flow { get; set; }

    [JsonPropertyName("table")]
    public RawModbusTable Table { get; set; }

    [JsonPropertyName("registerOffset")]
    public int RegisterOffset { get; set; }

    [JsonPropertyName("valueType")]
    public RawRegisterValueType ValueType { get; set; }

    [JsonPropertyName("byteOrder")]
    public RawByteOrder ByteOrder { get; set; }

    [JsonPropertyName("wordOrder")]
    public RawWordOrder WordOrder { get; set; }

    [JsonPropertyName("codecKind")]
    public RawCodecKind CodecKind { get; set; }

    /// <summary>
    /// The default scale of 1.0 is set explicitly because a missing field would otherwise read as
    /// zero, while Offset can rely on its natural default of 0.
    /// </summary>
    [JsonPropertyName("scale")]
    public double Scale { get; set; } = 1.0;

    [JsonPropertyName("offset")]
    public double Offset { get; set; }

    /// <summary>
    /// This UnitId is a string naming an engineering unit, defaulting to "unitless", and is
    /// unrelated to the byte UnitId on a device definition.
    /// </summary>
    [JsonPropertyName("unitId")]
    public string UnitId { get; set; } = "unitless";

    [JsonPropertyName("unitSymbol")]
    public string UnitSymbol { get; set; } = string.Empty;

    /// <summary>
    /// Stored as a dimension name, as EngineeringUnitDefinition.Dimension holds it. The default is
    /// the unitless dimension, "None".
    /// </summary>
    [JsonPropertyName("dimension")]
    public string Dimension { get; set; } = EngineeringUnits.Unitless.Dimension;

    [JsonPropertyName("precision")]
    public double Precision { get; set; } = 0.01;

    [JsonPropertyName("access")]
    public ProtocolProjectionAccess Access { get; set; }

    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; set; }
}

public sealed class ProjectIntegrationDefinition
{
    [JsonPropertyName("projectId")]
    public string ProjectId { get; set; } = "water-loop";

    [JsonPropertyName("graph")]
    public VisualIntegrationGraphDocument Graph { get; set; } = new();

    /// <summary>
    /// Constant names are matched case-sensitively, so "Gain" and "gain" are two separate keys.
    /// </summary>
    [JsonPropertyName("constants")]
    public Dictionary<string, double> Constants { get; set; } = new(StringComparer.Ordinal);
}

public sealed class ProjectTimingPolicy
{
    /// <summary>
    /// A 100 ms cycle under simulation time is the default when the timing fields are missing.
    /// </summary>
    [JsonPropertyName("cycleMilliseconds")]
    public int CycleMilliseconds { get; set; } = 100;

    [JsonPropertyName("usesSimulationTime")]
    public bool UsesSimulationTime { get; set; } = true;

    [JsonPropertyName("physicalDelaysRequireBlocks")]
    public bool PhysicalDelaysRequireBlocks { get; set; } = true;
}

public sealed class ProjectOwnershipConfiguration
{
    [JsonPropertyName("ownerId")]
    public string OwnerId { get; set; } = "SystemIntegration";

    [JsonPropertyName("ownerKind")]
    public OutputOwnerKind OwnerKind { get; set; } = OutputOwnerKind.SystemIntegration;

    [JsonPropertyName("outputClaims")]
    public List<string> OutputClaims { get; set; } = [];
}

public sealed class ProjectScenarioInput
{
    [JsonPropertyName("systemPointId")]
    public string SystemPointId { get; set; } = string.Empty;

    [JsonPropertyName("dataType")]
    public SystemPointDataType DataType { get; set; }

    /// <summary>
    /// The value is kept as a raw JsonElement and read according to DataType; when the field is
    /// absent it stays a default element whose ValueKind is Undefined.
    /// </summary>
    [JsonPropertyName("value")]
    public JsonElement Value { get; set; }
}

public sealed class ProjectLegacySimulationSelection
{
    [JsonPropertyName("requiresUserChoice")]
    public bool RequiresUserChoice { get; set; }

    [JsonPropertyName("persistedMode")]
    public string PersistedMode { get; set; } = "off";

    [JsonPropertyName("migrationMessage")]
    public string MigrationMessage { get; set; } = string.Empty;
}

public sealed class ProjectMigrationRecord
{
    /// <summary>
    /// Defaults to the time the object is created, so a record read without this field carries its
    /// load time, not its migration time.
    /// </summary>
    [JsonPropertyName("timestampUtc")]
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("fromSchema")]
    public string FromSchema { get; set; } = string.Empty;

    [JsonPropertyName("toSchema")]
    public string ToSchema { get; set; } = "8.0";

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// The three safety switches default to true; ExpectedGraphRevision defaults to 0 and PreparedUtc
/// to DateTime.MinValue until set.
/// </summary>
public sealed class ProjectActivationSafetyDefinition
{
    [JsonPropertyName("policyVersion")]
    public string PolicyVersion { get; set; } = "1.0";

    [JsonPropertyName("expectedGraphRevision")]
    public int ExpectedGraphRevision { get; set; }

    [JsonPropertyName("preparedUtc")]
    public DateTime PreparedUtc { get; set; }

    [JsonPropertyName("requireCurrentCompiledDraft")]
    public bool RequireCurrentCompiledDraft { get; set; } = true;

    [JsonPropertyName("revalidateBeforeActivation")]
    public bool RevalidateBeforeActivation { get; set; } = true;

    [JsonPropertyName("preserveActivePlanOnFailure")]
    public bool PreserveActivePlanOnFailure { get; set; } = true;

    /// <summary>
    /// Empty until a fingerprint has been stored, so an empty string means no SHA-256 fingerprint
    /// was recorded.
    /// </summary>
    [JsonPropertyName("graphFingerprintSha256")]
    public string GraphFingerprintSha256 { get; set; } = string.Empty;
}

/// <summary>
/// A positional record whose values cannot change after construction, holding one finding with its
/// severity, code and message.
/// </summary>
public sealed record ProjectPackageDiagnostic(
    ProjectDiagnosticSeverity Severity,
    string Code,
    string Message);

/// <summary>
/// Pairs the overall outcome with every diagnostic, so a caller can show warnings even when
/// Succeeded is true.
/// </summary>
public sealed record ProjectPackageValidationResult(
    bool Succeeded,
    IReadOnlyList<ProjectPackageDiagnostic> Diagnostics);
