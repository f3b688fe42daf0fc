/*
 * Identifier strings and option sets that describe a schedule preview: how capacity actions are
 * executed and how they limit demand, compressor and cooling families, diagnostic severities, how
 * phase values move between start and end, the project parameters a preview reads, and where a
 * value came from. PreviewSchedule and PreviewScheduleValidation in the same namespace interpret
 * the capacity, interpolation and parameter enums.
 */
namespace PidLab.Core.Preview;

public static class PreviewContract
{
    public const string Version = "1.0";
    public const string ModelVersion = "telrirel-plant-preview-v2";
    public const string ControllerImplementation = "CPID-workspace-v1";
}

/// <summary>
/// Validation needs no binding details for PreviewOnly; any other value needs request and accepted
/// points, an owner, a release command, a loss behaviour and a positive finite acknowledgement
/// timeout.
/// </summary>
public enum PreviewCapacityExecution
{
    PreviewOnly,
    InternalController,
    ExternalController
}

public enum PreviewCapacityMode
{
    /// <summary>
    /// Must keep the same order as KiltechDemandEventMode; the schedule casts between the two by
    /// numeric value.
    /// </summary>
    Cap,
    /// <summary>
    /// Validation rejects a DemandPercent on HoldLast, while Cap and HoldFixed need a finite value
    /// from 0 to 100.
    /// </summary>
    HoldLast,
    HoldFixed
}

public enum PreviewCompressorFamily
{
    /// <summary>
    /// Unknown is the zero member, so a default-initialized value reads as Unknown.
    /// </summary>
    Unknown,
    TT,
    VT
}

public enum PreviewCoolingType
{
    /// <summary>
    /// Unknown is the zero member here too, giving the default value.
    /// </summary>
    Unknown,
    AirCooled,
    WaterCooled
}

/// <summary>
/// PreviewScheduleValidation only emits Error; the other severities are not produced there.
/// </summary>
public enum PreviewDiagnosticSeverity
{
    Information,
    MissingInput,
    Unsupported,
    Error
}

public enum PreviewInterpolation
{
    /// <summary>
    /// Step gives a fraction of 1, so the phase's end value applies for its whole length; Ramp
    /// moves linearly from start to end.
    /// </summary>
    Step,
    Ramp
}

/// <summary>
/// PreviewSchedule reads AmbientCelsius and CondenserEnteringCelsius as fallbacks when a phase
/// gives no start value.
/// </summary>
public enum PreviewParameter
{
    DesignLoadKw,
    TargetCelsius,
    InitialWaterCelsius,
    WaterVolumeLitres,
    EvaporatorFlowKgPerSecond,
    CondenserFlowKgPerSecond,
    FluidHeatCapacityKjPerKgK,
    FluidDensityKgPerM3,
    TotalElectricalPowerKw,
    FanPowerKw,
    OtherAuxiliaryPowerKw,
    AmbientCelsius,
    CondenserEnteringCelsius,
    ScanSeconds,
    TtStartupPercent,
    VtStartupPercent,
    StartupSeconds,
    RisePercentPerSecond,
    FallPercentPerSecond,
    InitialCompressors,
    StageUpSeconds,
    StageDownSeconds,
    SettlingSeconds,
    MinimumOnSeconds,
    MinimumOffSeconds,
    StageUpPercent,
    StageDownRemainingPercent,
    MinimumRunningPercent,
    MinimumTemperatureCelsius,
    TemperatureMarginKelvin,
    MaximumPullDownKelvinPerMinute,
    PowerLimitKw,
    SensorSeconds,
    ActuatorSeconds,
    EvaporatorReturnResponseSeconds,
    CondenserLeavingResponseSeconds,
    MinimumEvaporatorFlowPercent,
    EvaporatorFlowResponseSeconds,
    /// <summary>
    /// Kiltech staging inputs the TelteRex project adapter captures and checks; the engine above
    /// does not read them.
    /// </summary>
    PlannedCapacityIncreaseFeedforwardKw,
    EvaporatorFlowSharingExponent,
    PartLoadFluidTargetCelsius,
    CoolingEnableCelsius,
    CoolingDisableCelsius,
    StagingTargetTemperatureCelsius,
    StagingPollSeconds,
    StagingActivationTimeSeconds,
    StagingMinOnHoldSeconds,
    StagingMinOffHoldSeconds,
    StageUpRemainingPercent,
    StageUpDesiredOverPercent,
    StageDownDesiredUnderPercent,
    StagingForceCapacityOverrideSeconds,
    TransferOverlapSeconds
}

public enum PreviewValueOrigin
{
    Unavailable,
    Project,
    Assumption
}
