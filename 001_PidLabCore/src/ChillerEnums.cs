/*
 * Shared option sets for the chiller simulation: the constraint currently limiting capacity,
 * cooling type, test and compressor phases, compressor model, control mode, controller algorithm
 * and unit system. No member has an explicit number, so reordering members changes their
 * underlying integer values.
 */
namespace PidLab.Core;

public enum ChillerConstraint
{
    None,
    Startup,
    Ramp,
    Power,
    Temperature,
    PullDown,
    Capacity,
    MinimumRun,
    RestartDelay,
    StageDelay,
    Manual,
    LowTemperatureStop,
    NoFeasibleStart,
    ScheduledStop,
    StageStability,
    DemandLimit
}

public enum ChillerCoolingType
{
    WaterCooled,
    AirCooled
}

public enum ChillerTestPhase
{
    Manual,
    Starting,
    Increasing,
    Running,
    ShuttingDown,
    Complete
}

public enum CompressorModel
{
    TT,
    VTX
}

public enum CompressorPhase
{
    Off,
    Starting,
    Running
}

public enum ControlMode
{
    P,
    PI,
    PID
}

public enum ControllerAlgorithm
{
    Parallel,
    Kiltech
}

public enum UnitSystem
{
    Metric,
    Imperial
}
