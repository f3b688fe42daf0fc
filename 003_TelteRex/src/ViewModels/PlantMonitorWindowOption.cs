namespace TelteRex.ViewModels;

/// <summary>
/// One choice of trend window length, in seconds, with its display text.
/// </summary>
public sealed record PlantMonitorWindowOption(double Seconds, string Label);
