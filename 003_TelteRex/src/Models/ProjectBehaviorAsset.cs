
namespace TelteRex.Models;

/// <summary>
/// Recomputable, non-secret compressor-behavior material owned by a project.
/// Profile definitions, GUIDs, restrictions, control settings and refrigeration
/// design are intentionally absent; Setup prose is retained and backup-protected
/// but not copied here because it can be permanent-installation operating context.
/// The exact table is retained for audit and reselect-to-recompute only -- never
/// replayed into physics by CLONE or package checkout.
/// </summary>
public sealed class ProjectBehaviorAsset
{
    /// <summary>
    /// Null when no compressor number is assigned.
    /// </summary>
    public int? CompressorNumber { get; set; }
    public CompressorBehaviorIdentity Identity { get; set; } = CompressorBehaviorIdentity.Unknown;
    public CompressorBehaviorTableSourceMode SourceMode { get; set; }
    /// <summary>
    /// Hash recorded alongside the retained table.
    /// </summary>
    public string TableSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Exact table text kept for audit and recomputation on reselection, not replayed into physics.
    /// </summary>
    public string? TableJson { get; set; }
    public CompressorModelProfile? ModelProfile { get; set; }
}
