namespace TelteRex.ViewModels;

/// <summary>One value offered by the designer's enumeration editor for a constant.</summary>
public sealed class PlantSystemEnumerationChoice;
