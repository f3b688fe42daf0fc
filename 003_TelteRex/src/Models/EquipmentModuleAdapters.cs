/*
 * Declares plant equipment kinds, modular endpoint target kinds and the two module water sides.
 */
namespace TelteRex.Models;

public enum PlantEquipmentKind
{
    Compressor,
    Io,
    Other
}

public enum ModularEndpointTargetKind
{
    Equipment,
    Io
}

public enum ModuleWaterSide
{
    Evaporator,
    Condenser
}
