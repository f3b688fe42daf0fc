using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Saved form of a protocol channel; the transport settings stay as named text values.
/// </summary>
public sealed class ProjectProtocolChannelDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("protocol")]
    public ProtocolKind Protocol { get; set; }

    [JsonPropertyName("mode")]
    public ProtocolChannelMode Mode { get; set; }

    [JsonPropertyName("transportSettings")]
    public Dictionary<string, string> TransportSettings { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Saved form of a protocol endpoint; the channel, map profile, system object and equipment are
/// referenced by id. EquipmentDeviceId stays null when no equipment is linked.
/// </summary>
public sealed class ProjectProtocolEndpointDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("channelId")]
    public string ChannelId { get; set; } = string.Empty;

    [JsonPropertyName("unitId")]
    public byte UnitId { get; set; } = 1;

    [JsonPropertyName("mapProfileId")]
    public string MapProfileId { get; set; } = string.Empty;

    [JsonPropertyName("systemObjectId")]
    public string SystemObjectId { get; set; } = string.Empty;

    [JsonPropertyName("equipmentDeviceId")]
    public string? EquipmentDeviceId { get; set; }

    [JsonPropertyName("holdingRegisterCount")]
    public int HoldingRegisterCount { get; set; }

    [JsonPropertyName("inputRegisterCount")]
    public int InputRegisterCount { get; set; }

    [JsonPropertyName("coilCount")]
    public int CoilCount { get; set; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
}

public sealed class ProjectProtocolMapProfileDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("revision")]
    public int Revision { get; set; } = 1;

    /// <summary>
    /// Null means the profile is not tied to one kind of system object.
    /// </summary>
    [JsonPropertyName("targetSystemObjectKind")]
    public SystemObjectKind? TargetSystemObjectKind { get; set; }

    [JsonPropertyName("provenance")]
    public ProjectProtocolMapProfileProvenance? Provenance { get; set; }

    [JsonPropertyName("compatibleEquipmentProfiles")]
    public List<ProjectEquipmentProfileCompatibilityDefinition> CompatibleEquipmentProfiles { get; set; } = [];

    [JsonPropertyName("entries")]
    public List<ProjectProtocolMapEntryDefinition> Entries { get; set; } = [];
}

/// <summary>
/// Where a map profile came from; SourceType holds one of ProtocolMapProfileSourceTypes and
/// defaults to Custom.
/// </summary>
public sealed class ProjectProtocolMapProfileProvenance
{
    [JsonPropertyName("sourceType")]
    public string SourceType { get; set; } = ProtocolMapProfileSourceTypes.Custom;

    [JsonPropertyName("manufacturer")]
    public string Manufacturer { get; set; } = string.Empty;

    [JsonPropertyName("productFamily")]
    public string ProductFamily { get; set; } = string.Empty;

    [JsonPropertyName("firmware")]
    public string Firmware { get; set; } = string.Empty;

    [JsonPropertyName("sourceDocument")]
    public string SourceDocument { get; set; } = string.Empty;

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// Equipment profile revisions a map profile accepts; a null MaximumRevision leaves the range open.
/// </summary>
public sealed class ProjectEquipmentProfileCompatibilityDefinition
{
    [JsonPropertyName("profileId")]
    public string ProfileId { get; set; } = string.Empty;

    [JsonPropertyName("minimumRevision")]
    public int MinimumRevision { get; set; } = 1;

    [JsonPropertyName("maximumRevision")]
    public int? MaximumRevision { get; set; }
}

/// <summary>
/// Saved equipment connection; Transport names the protocol family and ConnectionType the link
/// (TCP or RTU).
/// </summary>
public sealed class ProjectConnectionDefinition
{
    [JsonPropertyName("stableId")]
    public string StableId { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("transport")]
    public string Transport { get; set; } = string.Empty;

    [JsonPropertyName("connectionType")]
    public string ConnectionType { get; set; } = string.Empty;

    [JsonPropertyName("ipAddress")]
    public string IpAddress { get; set; } = string.Empty;

    [JsonPropertyName("tcpPort")]
    public int TcpPort { get; set; }

    [JsonPropertyName("serialPortName")]
    public string SerialPortName { get; set; } = string.Empty;

    [JsonPropertyName("baudRate")]
    public int BaudRate { get; set; }

    [JsonPropertyName("dataBits")]
    public int DataBits { get; set; }

    [JsonPropertyName("parity")]
    public string Parity { get; set; } = string.Empty;

    [JsonPropertyName("stopBits")]
    public string StopBits { get; set; } = string.Empty;
}

/// <summary>
/// Binds a System Signal to an equipment point; the value is scaled as value * Scale + Offset.
/// </summary>
public sealed class ProjectEquipmentBindingDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("signalId")]
    public string SignalId { get; set; } = string.Empty;

    [JsonPropertyName("equipmentPointId")]
    public string EquipmentPointId { get; set; } = string.Empty;

    [JsonPropertyName("direction")]
    public EquipmentBindingDirection Direction { get; set; }

    [JsonPropertyName("scale")]
    public double Scale { get; set; } = 1;

    [JsonPropertyName("offset")]
    public double Offset { get; set; }

    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

/// <summary>
/// Outcome of loading or saving a map-profile file; Profile is null unless a profile was read.
/// </summary>
public sealed record ProtocolMapProfileFileOperationResult(
    bool Succeeded,
    string Message,
    ProjectProtocolMapProfileDefinition? Profile,
    IReadOnlyList<ProtocolProjectionDiagnostic> Diagnostics);
