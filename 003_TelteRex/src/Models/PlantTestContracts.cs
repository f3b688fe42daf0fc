/*
 * Declares the vocabulary of plant tests: outcomes, stimulus interpolation, acceptance criterion
 * kinds and severities, condenser types, diagnostics, evidence compatibility, process and run
 * states, and the states and settings of tuning studies. None of these enums sets explicit values,
 * so inserting a member shifts the number of every later one.
 */
namespace TelteRex.Models;

/// <summary>
/// NotRun comes first, so it is the default for an unset outcome.
/// </summary>
public enum PlantTestOutcome
{
    NotRun,
    Pass,
    Watch,
    Fail,
    Incomplete
}

public enum PlantTestInterpolation
{
    Step,
    Ramp,
    Linear
}

/// <summary>
/// Declarative acceptance rule evaluated from immutable stimulus and timestamped output data.
/// Names and categories are deliberately absent; each kind is executed from declared parameters.
/// </summary>
public enum PlantTestCriterionKind
{
    StartupReadyWithinSeconds,
    LeavingTemperatureWithinBand,
    EvaporatorDeltaWithinBand,
    EvaporatorFlowWithinDesignBand,
    RefrigerantLevelWithinBand,
    CondenserDeltaWithinBand,
    KeyedSystemSignalWithinBand,
    NoActiveAlarmsOrFaults,
    NoStaleCriticalPoints,
    NoOwnershipConflicts,
    NoRuntimeFailures,
    MachineCoolingWithinBand,
    BuildingSupplyTemperatureWithinBand,
    ModuleStartSequence,
    ScheduledModuleFault,
    EwtSetpointTracking
}

public enum PlantTestCriterionSeverity
{
    Watch,
    Fail
}

public enum PlantTestCondenserType
{
    WaterCooled,
    AirCooled
}

public enum PlantTestAnalysisSeverity
{
    Information,
    Warning,
    Error
}

public enum PlantTestDiagnosticSeverity
{
    Information,
    Warning,
    Error
}

public enum PlantTestEvidenceCompatibility
{
    ObservationOnly,
    ReplayCompatible,
    Incompatible
}

/// <summary>
/// Reuses the pass, watch, fail and incomplete names from PlantTestOutcome but puts NotAvailable
/// first and orders the members differently, so the two enums can't be cast into each other by
/// number.
/// </summary>
public enum PlantTestModbusAcceptanceState
{
    NotAvailable,
    Incomplete,
    Pass,
    Watch,
    Fail
}

/// <summary>
/// Mixes schedule states with Entering, Holding, Returning and ObservingRecovery, which are the
/// same names AlarmFaultInjectionPhase uses, and with final verdicts such as Passed and Skipped.
/// </summary>
public enum PlantTestProcessState
{
    Draft,
    Upcoming,
    Active,
    Paused,
    Elapsed,
    Interrupted,
    NotReached,
    Entering,
    Holding,
    Returning,
    Released,
    ObservingRecovery,
    Passed,
    Failed,
    Incomplete,
    Skipped
}

public enum PlantTestProcessView
{
    Plan,
    Run,
    Manual
}

public enum PlantTestRunState
{
    Draft,
    Ready,
    Running,
    Paused,
    Stopping,
    Completed,
    Aborted,
    Failed
}

public enum PlantTestTuningJobState
{
    Pending,
    Starting,
    Running,
    Paused,
    CancelRequested,
    Cancelled,
    BudgetExpired,
    Interrupted,
    Completed,
    Failed
}

public enum PlantTestTuningObjectiveProfile
{
    CapacityTracking,
    Balanced,
    ValidationRobust
}

public enum PlantTestTuningParameterKind
{
    Constant,
    BlockParameter,
    ResetValue
}

public enum PlantTestTuningSearchProfile
{
    Quick,
    Balanced,
    Thorough
}

public enum PlantTestTuningStudyMode
{
    SingleParameterScreen,
    ValidatedCoordinateSearch
}
