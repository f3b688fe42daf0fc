namespace TelteRex.Models;

/// <summary>Exposes one explicitly typed reusable-block boundary port.</summary>
public sealed record ReusableBlockPortDefinition(
    string Name,
    ReusableSignalType Type,
    string Dimension,
    bool Optional = false);
