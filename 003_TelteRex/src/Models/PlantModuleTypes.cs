/*
 * Holds plant module type names as string constants and declares topology diagnostic severities.
 */
namespace TelteRex.Models;

/// <summary>
/// Because these values are const, they are copied into any code that uses them, so changing one
/// requires that code to be rebuilt.
/// </summary>
public static class PlantModuleTypes
{
    public const string Plant = "Plant";
    public const string Legacy = "Legacy";
    public const string WaterSystem = "WaterSystem";
    public const string WaterLoop = "WaterLoop";
    public const string WaterConfirmation = "WaterConfirmation";
    public const string AlarmOutputs = "AlarmOutputs";
    public const string Circuit = "Circuit";
    public const string Economizer = "Economizer";
    public const string ProtocolAdapter = "ProtocolAdapter";
    public const string SignalFixture = "SignalFixture";
}

public enum PlantTopologyDiagnosticSeverity
{
    Information,
    Warning,
    Error
}
