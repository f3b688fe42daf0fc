namespace TelteRex.ViewModels;

/// <summary>
/// Immutable description of one signal; records with equal fields compare equal.
/// </summary>
public sealed record SystemContextSignal(string Id, string Name, string Role, string Unit);
