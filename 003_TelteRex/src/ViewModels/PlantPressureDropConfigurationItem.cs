namespace TelteRex.ViewModels;

/// <summary>The designer's evaporator or condenser pressure-drop settings.</summary>
public sealed class PlantPressureDropConfigurationItem;
