namespace TelteRex.ViewModels;

/// <summary>One selectable channel in an "assign mapping via UI" prompt.</summary>
/// <param name="Id">Identifier reported back to the prompt's owner when this
/// choice is selected.</param>
/// <param name="Label">Human-readable label shown to the engineer.</param>
public sealed record EngineeringChannelChoice(string Id, string Label);
