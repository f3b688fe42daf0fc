/*
 * Two immutable records hold a preview sample: the positional parameters carry the core readings
 * and the controller state, the init-only properties add the controller terms and capacity
 * details, and each sample holds a list of per-compressor samples.
 */
using System.Collections.Immutable;

namespace PidLab.Core.Preview;

/// <summary>
/// Nullable positional values can stay null when no reading exists, while the non-nullable
/// init-only doubles below default to zero.
/// </summary>
public sealed record PreviewSample(
    double Seconds,
    string PhaseId,
    double? LeavingCelsius,
    double? TargetCelsius,
    double? ThermalLoadKw,
    double? RequestedDemandPercent,
    double? SelectedDemandPercent,
    double? DeliveredCoolingKw,
    string ControllerState,
    string LimitingReason)
{
    public bool ControlScan { get; init; }

    public bool EnableRequest { get; init; }

    public double? AmbientCelsius { get; init; }

    public double? CondenserEnteringCelsius { get; init; }

    public double ElectricalPowerKw { get; init; }

    public double MeasuredCelsius { get; init; }

    public double P { get; init; }

    public double I { get; init; }

    public double D { get; init; }

    public double Bias { get; init; }

    public double RawRequestPercent { get; init; }

    /// <summary>
    /// Starts as an empty string, whereas CapacityActionId has no initializer and stays null unless
    /// set.
    /// </summary>
    public string HoldReason { get; init; } = "";

    public string CapacityActionId { get; init; }

    public double? CapacityLimitPercent { get; init; }

    public double CapacityActionRemainingSeconds { get; init; }

    public double LegacySlopeCelsiusPerMinute { get; init; }

    public double LegacyHandIncrement { get; init; }

    public ChillerStagingReading Staging { get; init; }

    /// <summary>
    /// The Empty default avoids a default ImmutableArray, which throws when enumerated.
    /// </summary>
    public ImmutableArray<PreviewCompressorSample> Compressors { get; init; }
        = ImmutableArray<PreviewCompressorSample>.Empty;
}

public sealed record PreviewCompressorSample(
    string DeviceId,
    int Number,
    CompressorPhase State,
    double CommandPercent,
    int Starts,
    double RequestedCoolingKw,
    double ElectricalPowerKw);
