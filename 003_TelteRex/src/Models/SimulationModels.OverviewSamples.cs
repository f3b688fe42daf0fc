
/*
 * Immutable records for a timed overview snapshot, where nullable numbers let any single reading
 * be absent. OverviewSample gathers plant values with per-compressor, per-module and
 * register-write arrays, plus optional campus and controller-input parts.
 */
namespace TelteRex.Models;

public sealed record OverviewSample(double Seconds, DateTime TimestampUtc, string? PhaseId,
    double? EnteringCelsius, double? LeavingCelsius, double? TargetCelsius, double? LoadKw,
    double? CoolingKw, double? PowerKw, OverviewCompressorSample[] Compressors,
    OverviewCampusSample? Campus = null,
    OverviewRegisterWrite[]? Writes = null, long OmittedWrites = 0,
    OverviewControllerInputs? ControllerInputs = null)
{
    /// <summary>
    /// Each positional property is redeclared with an init accessor and seeded from its constructor
    /// parameter, so deconstruction and `with` copies behave as they would with generated
    /// properties.
    /// </summary>
    public double Seconds { get; init; } = Seconds;
    public DateTime TimestampUtc { get; init; } = TimestampUtc;
    public string? PhaseId { get; init; } = PhaseId;
    public double? EnteringCelsius { get; init; } = EnteringCelsius;
    public double? LeavingCelsius { get; init; } = LeavingCelsius;
    public double? TargetCelsius { get; init; } = TargetCelsius;
    public double? LoadKw { get; init; } = LoadKw;
    public double? CoolingKw { get; init; } = CoolingKw;
    public double? PowerKw { get; init; } = PowerKw;
    public OverviewCompressorSample[] Compressors { get; init; } = Compressors;
    public OverviewCampusSample? Campus { get; init; } = Campus;
    public OverviewRegisterWrite[]? Writes { get; init; } = Writes;
    public long OmittedWrites { get; init; } = OmittedWrites;
    public OverviewControllerInputs? ControllerInputs { get; init; } = ControllerInputs;
    /// <summary>
    /// Modules and the two modeled temperatures are not constructor parameters, so only an object
    /// initializer or `with` can set them; Modules starts as an empty array rather than null.
    /// </summary>
    public OverviewModuleSample[] Modules { get; init; } = [];
    public double? ModeledEnteringCelsius { get; init; }
    public double? ModeledLeavingCelsius { get; init; }
}

/// <summary>
/// All three parameters default to null, so an instance may carry any subset of these inputs.
/// </summary>
public sealed record OverviewControllerInputs(ushort[]? TemperatureRaw = null,
    double? PvCelsius = null, double? EffectiveSetpointCelsius = null);

public sealed record OverviewModuleDefinition(string Id, string Label, string Name,
    double? DesignCapacityKw);

/// <summary>
/// Every reading may be null, but Quality is always present.
/// </summary>
public sealed record OverviewModuleSample(string Id, double? EnteringCelsius,
    double? LeavingCelsius, double? DeliveredCoolingKw, double? CompressorPowerKw,
    double? FlowKgPerSecond, SystemPointQuality Quality);
