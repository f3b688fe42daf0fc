using PidLab.Core;

namespace TelteRex.Models;

/// <summary>
/// Valid compressor references paired with their authoring definition.
/// </summary>
public sealed record ModularCompressorPoint(
    ProjectCompressorPointReference Reference,
    string ModuleId,
    string DisplayPath,
    SystemPointDefinition Point);

/// <summary>
/// An edge from a compressor writer's source path to its target path.
/// </summary>
public sealed record ModularCompressorConnection(
    string WriterNodeId,
    string SourcePath,
    string TargetPath);
