namespace TelteRex.ViewModels;

/// <summary>
/// One entry of the Home circuit filter; number 0 stands for all circuits.
/// </summary>
public sealed record HomeCircuitOption(int Number, string Label);
