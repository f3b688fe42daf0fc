/*
 * Declares two immutable positional records: one indexed, timed sample of load, chiller readiness,
 * flow and entering temperature, and one vessel gate's output ids, level-percent limits and mass
 * span.
 */
namespace TelteRex.Services;

internal sealed record PlantTestCandidatePhysicalSample(
    int Index,
    double ElapsedSeconds,
    double LoadKw,
    bool ChillerReady,
    double FlowKgPerSecond,
    double EnteringCelsius);

internal sealed record PlantTestCandidateVesselGateDefinition(
    string DisplayName,
    string LevelOutputId,
    string BoundaryResidualOutputId,
    double MinimumLevelPercent,
    double MaximumLevelPercent,
    double EffectiveLiquidMassSpanKg);
