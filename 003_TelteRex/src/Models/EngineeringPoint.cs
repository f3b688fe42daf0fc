/*
 * Declares engineering validation severities, runtime point value sources, and simulation mode
 * types, with Off as the default value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.Models;

public enum EngineeringValidationSeverity
{
    Info,
    Warning,
    Error
}

public enum RuntimePointSource
{
    DefaultIdleSeed,
    DerivedValueCalculation,
    ActiveSimulationModeOutput,
    ManualUiOverride,
    ExternalModbusWrite
}

public enum SimulationModeType
{
    Off,
    Formula,
    TableDriven,
    StateBased
}
