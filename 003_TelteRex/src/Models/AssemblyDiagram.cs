/*
 * Immutable records for a laid-out assembly diagram: overall size, a mode string, and lists of
 * nodes, edges and labels.
 */
namespace TelteRex.Models;

public sealed record AssemblySchematic(
    double Width,
    double Height,
    string Mode,
    IReadOnlyList<AssemblyDiagramNode> Nodes,
    IReadOnlyList<AssemblyDiagramEdge> Edges,
    IReadOnlyList<AssemblyDiagramLabel> Labels);

/// <summary>
/// Kind is "Text" unless a caller gives another.
/// </summary>
public sealed record AssemblyDiagramLabel(
    double X,
    double Y,
    double Width,
    string Text,
    string Kind = "Text");
