using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Member order runs from least to most severe, so a numeric comparison ranks diagnostics.
/// </summary>
public enum VisualGraphDiagnosticSeverity
{
    Information,
    Warning,
    Error
}

/// <summary>
/// Draft is the default, so a new graph starts uncompiled.
/// </summary>
public enum VisualGraphLifecycleState
{
    Draft,
    Compiled,
    Active,
    Invalid
}

/// <summary>
/// The raw register kinds read or write registers directly rather than named points.
/// </summary>
public enum VisualGraphNodeKind
{
    Equipment,
    SystemPoint,
    Constant,
    Block,
    Output,
    RawRegisterInput,
    RawRegisterOutput,
    /// <summary>Explanatory note on the canvas; compilers skip it and it produces no value.</summary>
    Comment
}

/// <summary>
/// One node of a visual integration graph. Kind decides which of the optional members apply: a
/// SystemPoint or Output node names SystemPointId, a Constant node carries Value, a Block node
/// BlockType with its Parameters, and the raw register kinds RawBinding with RawCodec. Members that
/// do not apply stay null.
/// </summary>
public sealed class VisualGraphNode
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("kind")] public VisualGraphNodeKind Kind { get; set; }
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("isCollapsed")] public bool IsCollapsed { get; set; }
    [JsonPropertyName("comment")] public string? Comment { get; set; }
    [JsonPropertyName("moduleId")] public string? ModuleId { get; set; }
    [JsonPropertyName("parentNodeId")] public string? ParentNodeId { get; set; }
    [JsonPropertyName("systemPointId")] public string? SystemPointId { get; set; }
    [JsonPropertyName("unitId")] public string? UnitId { get; set; }
    [JsonPropertyName("logicalRoleId")] public string? LogicalRoleId { get; set; }
    [JsonPropertyName("blockType")] public string? BlockType { get; set; }
    [JsonPropertyName("parameters")] public Dictionary<string, double> Parameters { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonPropertyName("expression")] public string? Expression { get; set; }
    [JsonPropertyName("statePolicy")] public string? StatePolicy { get; set; }
    [JsonPropertyName("value")] public double? Value { get; set; }
    [JsonPropertyName("resetValue")] public double? ResetValue { get; set; }
    [JsonPropertyName("ratedCapacityKw")] public double? RatedCapacityKw { get; set; }
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("refrigerant")] public string? Refrigerant { get; set; }
    [JsonPropertyName("compressorEnergyDeviceId")] public string? CompressorEnergyDeviceId { get; set; }
    [JsonPropertyName("compressorPoint")] public ProjectCompressorPointReference? CompressorPoint { get; set; }
    [JsonPropertyName("ioPoint")] public ProjectIoPointReference? IoPoint { get; set; }
    [JsonPropertyName("protocolAdapterId")] public string? ProtocolAdapterId { get; set; }
    [JsonPropertyName("rawBinding")] public RawRegisterBinding? RawBinding { get; set; }
    [JsonPropertyName("rawCodec")] public RawCodecConfiguration? RawCodec { get; set; }
}

/// <summary>
/// A directed link from an output port of one node to an input port of another.
/// </summary>
public sealed class VisualGraphLink
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("sourceNodeId")] public string SourceNodeId { get; set; } = string.Empty;
    [JsonPropertyName("sourcePort")] public string SourcePort { get; set; } = string.Empty;
    [JsonPropertyName("targetNodeId")] public string TargetNodeId { get; set; } = string.Empty;
    [JsonPropertyName("targetPort")] public string TargetPort { get; set; } = string.Empty;
    [JsonPropertyName("comment")] public string? Comment { get; set; }
}
