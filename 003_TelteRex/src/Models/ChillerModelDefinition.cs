using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// External multi-compressor chiller/model definition.
///
/// This is the logical model wrapper for a chiller comprising one or more independently
/// configurable compressors.  It intentionally does not contain TelteRex's runtime
/// CompressorProfile type; the Bridge owns runtime profile generation and validation.
/// </summary>
public sealed class ChillerModelDefinition
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Stored separately from Compressors and not derived from it, so the two can disagree in a
    /// loaded file.
    /// </summary>
    [JsonPropertyName("compressorCount")]
    public int CompressorCount { get; set; }

    /// <summary>
    /// Stable chiller staging/control concept. Implementations may support their own values
    /// here, but LeadLag remains the expected default use case.
    /// </summary>
    [JsonPropertyName("stagingMode")]
    public string StagingMode { get; set; } = "LeadLag";

    [JsonPropertyName("sharedVoltageBehavior")]
    public ChillerSharedVoltageBehavior SharedVoltageBehavior { get; set; } = new();

    [JsonPropertyName("controllerConnectionDefaults")]
    public ChillerControllerConnectionDefaults ControllerConnectionDefaults { get; set; } = new();

    /// <summary>
    /// Ordered compressor entries.  Duplicates EE1,EE2,EE3 are represented as distinct entries
    /// with distinct names/unit IDs and may intentionally have different runtime behavior.
    /// </summary>
    [JsonPropertyName("compressors")]
    public List<ChillerCompressorDefinition> Compressors { get; set; } = new();

    [JsonPropertyName("expectedOperatingScenarios")]
    public List<string> ExpectedOperatingScenarios { get; set; } = new();

    [JsonPropertyName("validationScenarios")]
    public List<ChillerValidationScenarioReference> ValidationScenarios { get; set; } = new();

    [JsonPropertyName("source")]
    public ChillerModelSource Source { get; set; } = new();
}

public sealed class ChillerSharedVoltageBehavior
{
    /// <summary>
    /// Stable system-supply concept.  Bridge/runtime integration can later consume this as a
    /// shared device/source pipeline.  This is not a Modbus voltage scale and has no object-model
    /// semantics.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "CommonSupply";

    /// <summary>
    /// Null means the definition gives no nominal voltage; zero would be a real value.
    /// </summary>
    [JsonPropertyName("nominalVoltage")]
    public double? NominalVoltage { get; set; }

    [JsonPropertyName("frequencyHz")]
    public int? FrequencyHz { get; set; }

    /// <summary>
    /// False by default, so per-compressor voltage overrides are off unless the JSON enables them.
    /// </summary>
    [JsonPropertyName("allowPerCompressorOverride")]
    public bool AllowPerCompressorOverride { get; set; }
}

public sealed class ChillerControllerConnectionDefaults
{
    /// <summary>
    /// Defaults for the controller side.  Individual compressors may override Unit ID, and future
    /// multi-endpoint integration may override host/port per compressor without changing this
    /// logical chiller schema.
    /// </summary>
    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "ModbusTcp";

    /// <summary>
    /// Loopback by default, so a definition that omits the address targets a controller on the
    /// local machine.
    /// </summary>
    [JsonPropertyName("ipAddress")]
    public string IpAddress { get; set; } = "127.0.0.1";

    /// <summary>
    /// Defaults to 502, the standard Modbus TCP port.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; } = 502;

    /// <summary>
    /// A byte, so unit IDs are limited to 0-255, and assigning them upward from here must not
    /// overflow past 255.
    /// </summary>
    [JsonPropertyName("startingUnitId")]
    public byte StartingUnitId { get; set; } = 1;
}

/// <summary>
/// One compressor entry of a chiller model: its name, its role in staging and the behaviour
/// identity its model profile and behaviour table resolve from.
/// </summary>
public sealed class ChillerCompressorDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    [JsonPropertyName("identity")]
    public CompressorBehaviorIdentity Identity { get; set; } = CompressorBehaviorIdentity.Unknown;
}

/// <summary>
/// Reference to a validation scenario of a chiller model; no member is read yet.
/// </summary>
public sealed class ChillerValidationScenarioReference
{
}

/// <summary>
/// Where a chiller model definition came from; no member is read yet.
/// </summary>
public sealed class ChillerModelSource
{
}
