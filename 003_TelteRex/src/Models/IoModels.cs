/*
 * Enums that tag where a value came from, report the water-loop integration's status, and pick
 * either holding the last good value or tracking entering temperature in three abnormal cases.
 */
using TelteRex.ViewModels;
using TelteRex.Services;

namespace TelteRex.Models;

public enum ValueSource
{
    Unknown,
    StateTableLookup,
    TableDrivenSimulation,
    FormulaCalculation,
    StateMachineDefault,
    ManualOverride,
    ModbusInput,
    TimingCalculation,
    TransitionBlend
}

// ── Water-loop integration status ───────────────────────────────────────

public enum WaterLoopIntegrationStatus
{
    Disabled,
    WaitingForInputs,
    NormalCooling,
    AllCompressorsOff,
    NoFlow,
    MinimumLeavingTemperatureLimited,
    InvalidInput,
    ManualOverride,
    Paused,
}

public enum WaterLoopAllCompressorsOffBehavior
{
    TrackEnteringTemperature,
    HoldLastGood,
}

public enum WaterLoopInvalidInputBehavior
{
    /// <summary>
    /// HoldLastGood comes first here and in the no-flow choice, so it is their zero default; the
    /// all-off choice defaults to tracking instead.
    /// </summary>
    HoldLastGood,
    TrackEnteringTemperature,
}

public enum WaterLoopNoFlowBehavior
{
    HoldLastGood,
    TrackEnteringTemperature,
}
