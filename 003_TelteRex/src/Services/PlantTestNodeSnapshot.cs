/*
 * Immutable point-in-time view of one plant test node: run and phase timing, load, the enable
 * request, evaporator and condenser water flows and temperatures, ambient, two design-flow
 * fallback flags, completion, and an optional building sample.
 */
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed record PlantTestNodeSnapshot(
    double ElapsedSeconds,
    double PhaseElapsedSeconds,
    string PhaseId,
    string PhaseName,
    double LoadPercent,
    double LoadKw,
    bool EnableRequested,
    double EvaporatorFlowPercent,
    double EvaporatorEnteringCelsius,
    double CondenserFlowPercent,
    double CondenserEnteringCelsius,
    double CondenserLeavingCelsius,
    double AmbientCelsius,
    bool UsedEvaporatorDesignFlowFallback,
    bool UsedCondenserDesignFlowFallback,
    bool IsComplete,
    PlantTestBuildingSample? Building = null)
{
    /// <summary>
    /// Placeholder state before any data: phase name "Waiting", condenser flow 100 percent, both
    /// fallback flags true, not complete, no building sample.
    /// </summary>
    public static PlantTestNodeSnapshot Empty { get; } = new(
        0.0,
        0.0,
        string.Empty,
        "Waiting",
        0.0,
        0.0,
        false,
        0.0,
        0.0,
        100.0,
        0.0,
        0.0,
        0.0,
        true,
        true,
        false);
}
