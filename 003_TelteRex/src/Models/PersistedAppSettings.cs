/*
 * Declares the plant condenser type and load archetype choices.
 */
namespace TelteRex.Models;

public enum PlantCondenserType
{
    AirCooled,
    WaterCooled
}

public enum PlantLoadArchetype
{
    DataCenter,
    Office,
    Production
}
