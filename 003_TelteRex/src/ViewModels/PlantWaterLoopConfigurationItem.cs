namespace TelteRex.ViewModels;

/// <summary>The designer's evaporator or condenser water-loop settings.</summary>
public sealed class PlantWaterLoopConfigurationItem;
