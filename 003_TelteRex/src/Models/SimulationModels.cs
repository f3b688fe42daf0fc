/*
 * Holds serializable settings and records shared across the program. Point dynamics settings map
 * model names to profiles of six signal groups, with optional per-state overrides. A portable
 * replay archive carries gzip data as Base64 plus hashes and frame counts, and its header and
 * record types describe what a replay stream contains. Verification and comparison types report
 * replay checks against tolerances. The remaining types store initial inputs, protocol words,
 * tuning-job locations and trend display preferences.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Windows.Data;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Security.Cryptography;
using TelteRex.Services;

namespace TelteRex.Models;
public class PointDynamicsSettings
{
    /// <summary>
    /// When the JSON lacks "enabled", the deserializer keeps the initializer value, so dynamics
    /// stay on unless they are explicitly disabled.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("defaultModel")]
    public string? DefaultModel { get; set; }

    /// <summary>
    /// Profiles are looked up by model name, and DefaultModel is nullable, so a missing default can
    /// be detected.
    /// </summary>
    [JsonPropertyName("models")]
    public Dictionary<string, PointDynamicsModelProfile> Models { get; set; } = new();
}

public class PointDynamicsModelProfile
{
    [JsonPropertyName("rpm")]
    public DynamicsGroupSettings RPM { get; set; } = new();

    [JsonPropertyName("power")]
    public DynamicsGroupSettings Power { get; set; } = new();

    [JsonPropertyName("pressure")]
    public DynamicsGroupSettings Pressure { get; set; } = new();

    [JsonPropertyName("temperature")]
    public DynamicsGroupSettings Temperature { get; set; } = new();

    [JsonPropertyName("electrical")]
    public DynamicsGroupSettings Electrical { get; set; } = new();

    [JsonPropertyName("other")]
    public DynamicsGroupSettings Other { get; set; } = new();

    /// <summary>
    /// PerState stays null when "perState" is omitted, unlike the six groups above, which default
    /// to empty instances.
    /// </summary>
    [JsonPropertyName("perState")]
    public Dictionary<string, PointDynamicsStateOverride>? PerState { get; set; }
}

/// <summary>
/// Every group here is nullable, so an override can carry only some groups, and the groups it omits
/// remain null.
/// </summary>
public class PointDynamicsStateOverride
{
    [JsonPropertyName("rpm")]
    public DynamicsGroupSettings? RPM { get; set; }

    [JsonPropertyName("power")]
    public DynamicsGroupSettings? Power { get; set; }

    [JsonPropertyName("pressure")]
    public DynamicsGroupSettings? Pressure { get; set; }

    [JsonPropertyName("temperature")]
    public DynamicsGroupSettings? Temperature { get; set; }

    [JsonPropertyName("electrical")]
    public DynamicsGroupSettings? Electrical { get; set; }

    [JsonPropertyName("other")]
    public DynamicsGroupSettings? Other { get; set; }
}

/// <summary>
/// Each value is nullable, so an unset limit or time constant stays null and can be told apart from
/// an explicit zero.
/// </summary>
public class DynamicsGroupSettings
{
    [JsonPropertyName("rateLimitUpPerSecond")]
    public double? RateLimitUpPerSecond { get; set; }

    [JsonPropertyName("rateLimitDownPerSecond")]
    public double? RateLimitDownPerSecond { get; set; }

    [JsonPropertyName("tauSeconds")]
    public double? TauSeconds { get; set; }
}
public sealed class ProjectIoInitialInputs
{
    [JsonPropertyName("temperatureCelsius")]
    public List<double> TemperatureCelsius { get; set; } = [];

    /// <summary>
    /// WhenWritingDefault skips this property when it is null, so the "temperatureProfile" key is
    /// left out of the output.
    /// </summary>
    [JsonPropertyName("temperatureProfile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IoTemperatureProfile? TemperatureProfile { get; set; }

    [JsonPropertyName("analogPercent")]
    public List<double> AnalogPercent { get; set; } = [];

    [JsonPropertyName("digital")]
    public List<bool> Digital { get; set; } = [];
}

/// <summary>
/// GzipBase64 holds compressed replay content as Base64 text, and UncompressedBytes records its
/// size before compression. CompressorFrames counts frames per int key, alongside GraphFrames for
/// the graph stream.
/// </summary>
public sealed class PortableReplayArchive
{
    public string SchemaVersion { get; set; } = "1.0";
    public string EngineBuildSha256 { get; set; } = "";
    public string ContentSha256 { get; set; } = "";
    public string GzipBase64 { get; set; } = "";
    public long GraphFrames { get; set; }
    public long UncompressedBytes { get; set; }
    public Dictionary<int, long> CompressorFrames { get; set; } = new();
    /// <summary>
    /// An empty reason string is the default, and the reason is kept as text beside the other
    /// fields.
    /// </summary>
    public string UnavailableReason { get; set; } = "";
}

internal sealed class PortableReplayHeader
{
    public Dictionary<string, ReusableNodeStateSnapshot> GraphState { get; set; } = new();
    public List<SystemConnectionDefinition> Connections { get; set; } = [];
    public List<SystemDeviceDefinition> Devices { get; set; } = [];
    public List<SystemPointDefinition> Points { get; set; } = [];
    public List<PortablePointBinding> Bindings { get; set; } = [];
    public List<SystemObjectDefinition> Objects { get; set; } = [];
    public List<SystemSignalDefinition> Signals { get; set; } = [];
    public List<SystemSignalCompatibilityAlias> Aliases { get; set; } = [];
    public Dictionary<int, BehaviorReplayState> Compressors { get; set; } = new();
}

internal sealed record PortablePointBinding(
    SystemPointId PointId,
    ModbusPointBinding Binding);

/// <summary>
/// Every member is optional, so one record type can carry a header, a graph frame or a behavior
/// frame tagged with a compressor number.
/// </summary>
internal sealed class PortableReplayRecord
{
    public PortableReplayHeader? Header { get; set; }
    public PlantTestReplayFrame? Graph { get; set; }
    public int CompressorNumber { get; set; }
    public BehaviorReplayFrame? Behavior { get; set; }
}

public sealed class PortableReplayVerification
{
    public bool Succeeded { get; set; }
    /// <summary>
    /// A new instance reads as not verified: Succeeded is false and Status is "Unavailable" until
    /// they are set.
    /// </summary>
    public string Status { get; set; } = "Unavailable";
    public string RunId { get; set; } = "";
    public string ReferenceIntegritySha256 { get; set; } = "";
    public string EngineBuildSha256 { get; set; } = "";
    /// <summary>
    /// The default is the UTC time at construction, not the time the check finishes.
    /// </summary>
    public DateTime VerifiedUtc { get; set; } = DateTime.UtcNow;
    public long GraphFrames { get; set; }
    public long CompressorFrames { get; set; }
    public string Detail { get; set; } = "";
    /// <summary>
    /// Default tolerances are 1e-8 absolute and 1e-9 relative.
    /// </summary>
    public double AbsoluteTolerance { get; set; } = 1.0e-8;
    public double RelativeTolerance { get; set; } = 1.0e-9;
    public Dictionary<string, ReplaySignalComparison> Signals { get; set; } = new();
}

public sealed class ReplaySignalComparison
{
    public long Samples { get; set; }
    public long Differences { get; set; }
    public double MaximumAbsoluteError { get; set; }
    public double MeanAbsoluteError { get; set; }
    public double RootMeanSquareError { get; set; }
    /// <summary>
    /// This value is nullable, so it can stay unset when no time of first difference is recorded.
    /// </summary>
    public double? FirstDifferenceSeconds { get; set; }
}

public sealed class ProjectProtocolInitialInput
{
    public string EndpointId { get; set; } = string.Empty;
    public string EntryId { get; set; } = string.Empty;
    public string MappingFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Words holds raw 16-bit register values.
    /// </summary>
    public List<ushort> Words { get; set; } = [];
}

public sealed class PlantTestTuningJobHandle
{
    public string JobDirectory { get; set; } = string.Empty;
    public string JobFilePath { get; set; } = string.Empty;
    public PlantTestTuningJobRequest Request { get; set; } = new();
    public PlantTestTuningJobProgress Progress { get; set; } = new();
}

public sealed class ProjectTrendPreferences
{
    public ProjectMonitorWorkspace? ControlMonitor { get; set; }

    /// <summary>
    /// Home trend preferences are stored per int key, and ControlMonitor is nullable, so a project
    /// can have none.
    /// </summary>
    public Dictionary<int, ProjectHomeTrendPreferences> HomeCompressors { get; set; } = new();
}

public sealed class ProjectHomeTrendPreferences
{
    /// <summary>
    /// A null list is distinct from an empty one, which would list no visible signals.
    /// </summary>
    public List<string>? VisibleSignals { get; set; }

    public bool ShowAxes { get; set; }

    public double WindowSeconds { get; set; }
}

/// <summary>
/// A positional record for one monitored signal: its unit, plot index, visibility, value range,
/// lock flag and an optional colour that defaults to null.
/// </summary>
public sealed record ProjectMonitorSignal(
    string Id,
    string Unit,
    int Plot,
    bool Visible,
    double Minimum,
    double Maximum,
    bool Locked,
    string? ColorHex = null);
