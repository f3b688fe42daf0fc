namespace TelteRex.Models;

/// <summary>
/// A per-equipment template exported from a working Engineering Panel.
///
/// Carries the integration configuration of one machine so the same setup can be started
/// on a rebuilt machine, or handed to another site, without re-keying fields. It is a thin
/// wrapper around <see cref="SystemIntegrationProjectPackage"/> that adds identifying
/// metadata so a template file is self-describing.
/// </summary>
public sealed class EngineeringEquipmentTemplate
{
    /// <summary>Template format version.</summary>
    public int Version { get; set; } = 1;

    /// <summary>Human-readable name.</summary>
    public string Name { get; set; } = "Equipment template";

    /// <summary>The machine configuration itself.</summary>
    public SystemIntegrationProjectPackage Package { get; set; } = new();
}
