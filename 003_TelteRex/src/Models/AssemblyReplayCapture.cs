using System.Collections.Generic;
using System.Text.Json.Serialization;
using PidLab.Core;

namespace TelteRex.Models;

public sealed record AssemblyReplayInput(
    string ModuleId,
    string PointId,
    double? Value,
    SystemPointQuality Quality,
    SystemPointValueSource Source,
    string Writer,
    System.DateTime TimestampUtc);

/// <summary>
/// SourceCelsius is left out of the written JSON when null, so captures without a source
/// temperature serialize as they did before the field existed.
/// </summary>
public sealed record AssemblyReplayLoad(double Kilowatts, double MassKg, double InitialCelsius,
    long Generation, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? SourceCelsius = null);

/// <summary>A load applied to a single machine of a multi-machine plant.</summary>
public sealed record AssemblyReplayIndependentLoad(
    string MachineId,
    double Kilowatts,
    double MassKg,
    double InitialCelsius,
    double LeavingSetpointCelsius,
    long Generation,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? SourceCelsius = null);

/// <summary>
/// One frame per recorded tick; Load is null when no plant-wide load was applied on that tick.
/// </summary>
public sealed record AssemblyReplayFrame(
    long Tick,
    List<AssemblyReplayInput> Changes,
    AssemblyReplayLoad? Load,
    string Checkpoint)
{
    /// <summary>Per-machine loads recorded for this frame; empty when none were applied.</summary>
    public List<AssemblyReplayIndependentLoad> IndependentLoads { get; init; } = new();
}

public sealed class AssemblyReplayCapture
{
    /// <summary>
    /// Stamped on every new capture through EngineVersion; a capture read from JSON keeps whatever
    /// version it was written with.
    /// </summary>
    public const string CurrentEngineVersion = "assembly-replay-6";
    public string SchemaVersion { get; set; } = "1.0";
    public string EngineVersion { get; set; } = CurrentEngineVersion;
    public string RunId { get; set; } = "";
    public string ActivationId { get; set; } = "";
    public string ConfigurationHash { get; set; } = "";
    public System.DateTime StartedWallUtc { get; set; }
    public int TickMilliseconds { get; set; }
    /// <summary>
    /// Tick at which the test began, counted in the same units as each frame's Tick.
    /// </summary>
    public long TestStartTick { get; set; }
    public List<AssemblyReplayFrame> Frames { get; set; } = new();
    /// <summary>
    /// False until recording finishes; UnavailableReason holds the cause when a capture cannot be
    /// used.
    /// </summary>
    public bool Complete { get; set; }
    public string UnavailableReason { get; set; } = "";
    public bool ExternalCommands { get; set; }
}

/// <summary>A catalogued assembly model parameter: the module that owns it, the parameter itself, and
/// a composed identity that is unique across every module in a project's multi-machine
/// assembly (module local parameter ids repeat across modules).</summary>
public sealed record AssemblyTuningParameter(string ModuleId, string ModuleName, PlantTestTuningParameterDescriptor Parameter)
{
    /// <summary>Module id and parameter id joined; unique across modules.</summary>
    public string Id => ModuleId + "/" + Parameter.Id;
    /// <summary>The module's name and the parameter's display name.</summary>
    public string Display => ModuleName + " / " + Parameter.DisplayName;
}
